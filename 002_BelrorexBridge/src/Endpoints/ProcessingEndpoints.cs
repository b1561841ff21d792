using System.Text.Json;
using Belrorex.Bridge.Contracts;
using Belrorex.Core;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Endpoints;
