/*
 * Immutable records carry XDS migration data: a document's identifiers and home, the identifiers
 * one submission needs, and a result flag saying whether the document was already registered.
 */
using Belrorex.Core;

namespace Belrorex.Migrate.Xds;

public sealed record XdsDocumentEntry(
    string UniqueId,
    string RepositoryUniqueId,
    string Home
);

public sealed record XdsSubmissionMetadata(
    string PatientId,
    string DocumentUniqueId,
    string SubmissionSetUniqueId,
    string SubmissionSetSourceId
) {
    /// <summary>
    /// One fixed instance, created once and shared through a get-only static property; value
    /// equality makes any record with these four strings equal to it.
    /// </summary>
    public static XdsSubmissionMetadata Anchor { get; } = new(
        "1c68a5e1-98c6-30a5-883a-db0a30be8258^^^&2.25.253713289387019454034613535040014958832&ISO",
        "2.25.253713289387019454034613535040014958832.1",
        "2.25.253713289387019454034613535040014958832.1.1",
        "2.25.253713289387019454034613535040014958832.2"
    );
}

public sealed record XdsSubmissionResult(
    bool AlreadyRegistered
);
