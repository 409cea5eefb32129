/*
 * Field-less MediatR notification declared without a body, so publishing it is the whole signal.
 */
using MediatR;

namespace Ixvanix.Requests.Notifications.Encryption;

public class AppLocked : INotification;
