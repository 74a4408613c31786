namespace DrareTor.Studio.ViewModels;

/// <summary>A message of the notification area.</summary>
public sealed record StudioNotificationViewModel(StudioNotificationLevel Level, string Message, DateTimeOffset CreatedAtUtc);
