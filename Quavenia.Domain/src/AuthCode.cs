/*
 * Five outcome codes with implicit values from 0, so a default value reads as Ok.
 */
namespace Quavenia.Domain;

public enum AuthCode
{
    Ok,
    Refused,
    Unavailable,
    RateLimited,
    Banned
}
