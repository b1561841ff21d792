using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Flock.Transitions;

namespace Belrorex.Bridge.Contracts;
