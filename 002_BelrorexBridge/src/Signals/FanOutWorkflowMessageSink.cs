namespace Belrorex.Bridge.Signals;
