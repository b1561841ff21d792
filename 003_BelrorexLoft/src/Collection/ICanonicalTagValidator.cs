/*
 * Contract validating either a candidate tag dictionary or a canonical identity into one result
 * type.
 */
namespace Belrorex.Loft.Collection;

public interface ICanonicalTagValidator
{
    TagValidationResult Validate(IReadOnlyDictionary<string, string> candidate);
    TagValidationResult Validate(CanonicalIdentity identity);
}
