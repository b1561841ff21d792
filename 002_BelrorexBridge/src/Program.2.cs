using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.IO;
using Belrorex.Bridge;
using Belrorex.Bridge.Endpoints;
using Belrorex.Bridge.Endpoints.Functional;
using Belrorex.Bridge.Services;
using Belrorex.Bridge.Signals;

namespace Belrorex.Bridge;
