namespace Belrorex.Bridge.Services;
