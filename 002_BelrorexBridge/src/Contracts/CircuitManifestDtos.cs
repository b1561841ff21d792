using Belrorex.Core.Vendors;

namespace Belrorex.Bridge.Contracts;
