using Belrorex.Core.Workflows;

namespace Belrorex.Bridge.Services;
