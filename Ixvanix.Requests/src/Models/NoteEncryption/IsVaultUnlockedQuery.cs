/*
 * Field-less MediatR query whose handler answers with a single bool.
 */
using MediatR;

namespace Ixvanix.Requests.Models.NoteEncryption;

public class IsVaultUnlockedQuery : IRequest<bool>
{
}
