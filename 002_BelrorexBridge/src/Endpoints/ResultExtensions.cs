using Belrorex.Core;

namespace Belrorex.Bridge.Endpoints;
