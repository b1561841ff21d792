using Belrorex.Bridge.Signals;
using Belrorex.Core;
using Belrorex.Core.Processing;

namespace Belrorex.Bridge.Services;
