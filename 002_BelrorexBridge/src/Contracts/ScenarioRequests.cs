using System.Text.Json;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Loft.Scenarios;

namespace Belrorex.Bridge.Contracts;
