using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Factory;
using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Endpoints;
