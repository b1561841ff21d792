using System.Collections.Concurrent;
using Belrorex.Core;
using Belrorex.Core.Factory;
using Belrorex.Core.Vendors.Unimed;

namespace Belrorex.Bridge.Services;
