using System.Text.Json;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Contracts;
