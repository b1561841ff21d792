/*
 * Contract that renders a service config document to text or writes it to a path.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Service;

public interface IServiceConfigWriter
{
    string Render(ServiceConfigDocument document);

    Result Write(ServiceConfigDocument document, string path);
}
