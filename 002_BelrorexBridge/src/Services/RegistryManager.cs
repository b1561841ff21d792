using Belrorex.Core.Factory;
using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Services;
