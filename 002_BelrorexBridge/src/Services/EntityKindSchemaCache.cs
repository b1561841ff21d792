using System.Collections.Concurrent;
using Belrorex.Core;

namespace Belrorex.Bridge.Services;
