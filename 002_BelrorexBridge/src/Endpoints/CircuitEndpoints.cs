using Belrorex.Bridge.Contracts;
using Belrorex.Core;

namespace Belrorex.Bridge.Endpoints;
