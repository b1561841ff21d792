using Belrorex.Bridge.Services;
using Belrorex.Core.Factory.Functional;
using Belrorex.Loft.Replay;

namespace Belrorex.Bridge.Endpoints.Functional;
