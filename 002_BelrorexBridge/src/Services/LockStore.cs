using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;
using Belrorex.Core.Domain;
using Belrorex.Core.Vendors;
using Belrorex.Core.Vendors.Unimed;

namespace Belrorex.Bridge.Services;
