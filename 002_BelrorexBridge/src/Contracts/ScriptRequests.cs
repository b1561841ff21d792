using System.Text.Json;

namespace Belrorex.Bridge.Contracts;
