using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;
using Belrorex.Core;

namespace Belrorex.Bridge.Services;
