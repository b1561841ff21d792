using Belrorex.Core.Factory.Functional;
using Belrorex.Core.Vendors.Unimed.Functional;
using Belrorex.Loft.Capture;
using Belrorex.Loft.Replay;
using Belrorex.Loft.Scenarios;

namespace Belrorex.Bridge.Contracts;
