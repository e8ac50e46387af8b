/*
 * Declares three persistence scopes: Session, Project and User.
 */
namespace CyvaZa.Core.Permissions;

public enum PersistenceScope
{
    /// <summary>
    /// As the first member, Session is this enum's default value.
    /// </summary>
    Session,
    Project,
    User,
}
