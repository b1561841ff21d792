using Belrorex.Core.Factory.Functional;
using Belrorex.Core.Vendors.Unimed.Functional;
using Belrorex.Loft.Replay;

namespace Belrorex.Bridge.Services;
