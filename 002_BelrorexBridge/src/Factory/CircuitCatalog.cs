using Belrorex.Core.Vendors.Unimed;

namespace Belrorex.Bridge.Factory;
