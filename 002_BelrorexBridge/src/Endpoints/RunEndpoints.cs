using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Workflows;
using Belrorex.Core.Workflows.Steps;
using Belrorex.Loft.Scenarios;
using Belrorex.Loft.Scenarios.Runs;

namespace Belrorex.Bridge.Endpoints;
