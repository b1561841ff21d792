using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Endpoints;
