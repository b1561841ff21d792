using Belrorex.Core.Factory.Functional;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Vendors.Unimed.Functional;
using Belrorex.Loft.Capture;

namespace Belrorex.Bridge.Contracts;
