/*
 * Contract that synchronously turns an observation subject into its canonical identity.
 */
namespace Belrorex.Loft.Collection;

public interface ICanonicalIdentityResolver
{
    CanonicalIdentity Resolve(ObservationSubject subject);
}
