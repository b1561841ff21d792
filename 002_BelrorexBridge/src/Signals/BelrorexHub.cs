using Microsoft.AspNetCore.SignalR;

namespace Belrorex.Bridge.Signals;
