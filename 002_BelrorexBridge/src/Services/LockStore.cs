using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;

namespace Belrorex.Bridge.Services;
