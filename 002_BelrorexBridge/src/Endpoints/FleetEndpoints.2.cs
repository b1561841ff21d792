using Belrorex.Bridge.Contracts;
using Belrorex.Core.Domain;
using Belrorex.Core.Factory;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Workflows;
using Belrorex.Core.Workflows.Steps;
using Belrorex.Loft.Replay;
using Belrorex.Loft.Scenarios;

namespace Belrorex.Bridge.Endpoints;
