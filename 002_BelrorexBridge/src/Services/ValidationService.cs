using Belrorex.Core;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Flock.Core;
using Belrorex.Flock.Validation;

namespace Belrorex.Bridge.Services;
