using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Core.Runtime;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Workflows;
using Belrorex.Core.Workflows.Steps;

namespace Belrorex.Bridge.Endpoints.Functional;
