using Belrorex.Core.Vendors;
using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Contracts;
