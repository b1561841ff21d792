using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Vendors.Unimed.Functional;

namespace Belrorex.Bridge.Endpoints.Functional;
