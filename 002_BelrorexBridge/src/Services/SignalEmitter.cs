using Belrorex.Bridge.Signals;
using Belrorex.Core;

namespace Belrorex.Bridge.Services;
