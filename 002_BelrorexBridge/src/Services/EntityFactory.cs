using System.Text.Json;
using Belrorex.Core.Factory;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Vendors.Unimed.Functional;

namespace Belrorex.Bridge.Services;
