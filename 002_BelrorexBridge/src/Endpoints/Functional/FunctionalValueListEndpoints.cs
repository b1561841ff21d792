using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Capture;

namespace Belrorex.Bridge.Endpoints.Functional;
