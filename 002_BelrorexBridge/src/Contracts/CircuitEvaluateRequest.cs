using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Contracts;
