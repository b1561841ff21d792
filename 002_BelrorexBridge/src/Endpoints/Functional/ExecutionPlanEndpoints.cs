using Belrorex.Bridge.Services;
using Belrorex.Core.Factory.Functional;

namespace Belrorex.Bridge.Endpoints.Functional;
