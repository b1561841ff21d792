using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;

namespace Belrorex.Bridge.Services;
