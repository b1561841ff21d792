using Belrorex.Bridge.Contracts;
using Belrorex.Core;
using Belrorex.Core.Factory;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Defs;
using Belrorex.Flock.Core.Default;
using Belrorex.Flock.Core.Extensions;
using Belrorex.Flock.Validation;

namespace Belrorex.Bridge.Endpoints;
