
namespace Belrorex.Bridge.Contracts;
