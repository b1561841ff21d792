namespace Belrorex.Bridge.Factory;
