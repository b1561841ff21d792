using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Vendors.Unimed.Functional;
using Belrorex.Loft.Capture;
using Belrorex.Loft.Scenarios.Runs;
using Belrorex.Loft.Replay;
using Belrorex.Loft.Scenarios;

namespace Belrorex.Bridge.Endpoints.Functional;
