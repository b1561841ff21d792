using Belrorex.Flock.Transitions;

namespace Belrorex.Bridge.Contracts;
