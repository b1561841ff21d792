using Belrorex.Core.Vendors.Unimed;
using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Factory;
