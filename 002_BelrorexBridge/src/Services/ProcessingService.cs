using Belrorex.Core;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Services;
