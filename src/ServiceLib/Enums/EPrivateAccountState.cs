namespace ServiceLib.Enums;

public enum EPrivateAccountState
{
    NotLoggedIn,
    Valid,
    Expired,
    TrafficExceeded,
    Disabled,
    NotActivated,
    Unauthorized,
    ApiError,
}
