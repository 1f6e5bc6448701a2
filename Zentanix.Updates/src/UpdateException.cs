/*
 * Carries an UpdateProblem alongside the message, so a caller can choose its response from the
 * kind of failure rather than from the text.
 */
namespace Zentanix.Updates;

/// <summary>
/// An error that says why the update failed, so the dialog can say what to do instead of a
/// message from the file system.
/// </summary>
public sealed class UpdateException(UpdateProblem problem, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public UpdateProblem Problem { get; } = problem;
}
