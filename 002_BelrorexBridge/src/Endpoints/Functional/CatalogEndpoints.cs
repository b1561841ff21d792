namespace Belrorex.Bridge.Endpoints.Functional;
