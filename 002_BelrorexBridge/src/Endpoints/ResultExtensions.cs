using Belrorex.Core;
using Belrorex.Flock.Core;

namespace Belrorex.Bridge.Endpoints;
