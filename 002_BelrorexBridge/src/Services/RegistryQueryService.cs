using Belrorex.Core.Factory;

namespace Belrorex.Bridge.Services;
