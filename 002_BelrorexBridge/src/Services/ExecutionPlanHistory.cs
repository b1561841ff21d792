using System.Collections.Concurrent;
using Belrorex.Core.Vendors.Unimed.Functional;
using Belrorex.Engine.Runtime;
using Belrorex.Loft.Scenarios.Runs;
using Belrorex.Loft.Replay;

namespace Belrorex.Bridge.Services;
