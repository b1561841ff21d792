using System.Text.Json;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;

namespace Belrorex.Bridge.Endpoints.Functional;
