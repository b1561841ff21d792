using Belrorex.Core;

namespace Belrorex.Bridge.Services;
