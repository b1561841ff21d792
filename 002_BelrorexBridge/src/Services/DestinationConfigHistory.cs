using System.Collections.Concurrent;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Services;
