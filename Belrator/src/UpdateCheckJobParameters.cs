/*
 * Has no members of its own; every parameter comes from BaseScheduledJobParameters.
 */
using Ixvanix.Common.Jobs;

internal sealed class UpdateCheckJobParameters : BaseScheduledJobParameters
{
}
