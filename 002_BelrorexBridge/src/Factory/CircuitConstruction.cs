using System.Text.Json;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Loft.Schema;

namespace Belrorex.Bridge.Factory;
