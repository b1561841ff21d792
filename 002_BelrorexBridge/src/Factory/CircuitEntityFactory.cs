using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Schema;
using Belrorex.Core.Domain;
using Belrorex.Core.Factory;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;
using Belrorex.Core.Vendors.Unimed.Functional;
using Belrorex.Core.Workflows.Steps;
using Belrorex.Core.Workflows;

namespace Belrorex.Bridge.Factory;
