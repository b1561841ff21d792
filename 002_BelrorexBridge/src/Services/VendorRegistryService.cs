using Belrorex.Core.Domain;
using Belrorex.Core.Factory;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Vendors.Unimed.Functional;
using Belrorex.Core.Workflows;
using Belrorex.Loft.Capture;
using Belrorex.Loft.Scenarios;
using Belrorex.Loft.Scenarios.Runs;
using Belrorex.Loft.Replay;
using Belrorex.Loft.Schema;

namespace Belrorex.Bridge.Services;
