using Belrorex.Core.Domain;
using Belrorex.Core.Vendors.Externals;

namespace Belrorex.Bridge.Services;
