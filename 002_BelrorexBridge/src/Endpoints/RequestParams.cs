using System.ComponentModel.DataAnnotations;

namespace Belrorex.Bridge.Endpoints;
