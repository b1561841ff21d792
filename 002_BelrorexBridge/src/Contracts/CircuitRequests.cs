using Belrorex.Core;
using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Contracts;
