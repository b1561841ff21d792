using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;

namespace Belrorex.Bridge.Contracts;
