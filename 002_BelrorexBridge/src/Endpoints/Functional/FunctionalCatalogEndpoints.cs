using Belrorex.Bridge.Contracts;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Workflows;
using Belrorex.Core.Workflows.Steps;
using Belrorex.Loft.Capture;

namespace Belrorex.Bridge.Endpoints.Functional;
