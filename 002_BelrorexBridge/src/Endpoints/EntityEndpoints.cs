using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Factory;

namespace Belrorex.Bridge.Endpoints;
