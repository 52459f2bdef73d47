namespace FendeTro.Models;

public enum TrustBadgeLevel { NewSite, Visited, Trusted }
