using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Core.Vendors.Externals;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Workflows.Steps;

namespace Belrorex.Bridge.Endpoints;
