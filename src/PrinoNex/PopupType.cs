/*
 * Lists the four kinds of popup message, from information to error.
 */
namespace PrinoNex;

public enum PopupType
{
    Info,
    Success,
    Warning,
    Error
}
