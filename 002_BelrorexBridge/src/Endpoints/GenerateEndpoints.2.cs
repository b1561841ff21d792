using System.Text.Json;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Domain;
using Belrorex.Core.Generation;
using Belrorex.Core.Vendors.Example;
using Belrorex.Core.Vendors.Unimed;

namespace Belrorex.Bridge.Endpoints;
