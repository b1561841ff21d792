namespace Belrorex.Bridge.Contracts;
