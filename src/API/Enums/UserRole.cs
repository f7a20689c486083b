/*
 * Two roles numbered from 1; default 0 matches neither.
 */
namespace CalsaLor.API.Enums;

public enum UserRole
{
    Admin = 1,
    Conveniencia = 2,
}
