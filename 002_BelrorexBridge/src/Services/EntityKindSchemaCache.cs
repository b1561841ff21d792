using System.Collections.Concurrent;
using Belrorex.Core;
using Belrorex.Core.Factory;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Flock.Core.Defs;
using Belrorex.Flock.Validation;

namespace Belrorex.Bridge.Services;
