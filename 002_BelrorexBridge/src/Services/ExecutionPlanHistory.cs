using System.Collections.Concurrent;

namespace Belrorex.Bridge.Services;
