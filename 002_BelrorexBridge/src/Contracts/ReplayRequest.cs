using System.Text.Json;
using Belrorex.Core.Processing;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Loft.Replay;

namespace Belrorex.Bridge.Contracts;
