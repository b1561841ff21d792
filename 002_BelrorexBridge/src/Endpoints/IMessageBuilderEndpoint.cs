namespace Belrorex.Bridge.Endpoints;
