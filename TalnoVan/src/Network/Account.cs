/*
 * Network records for sessions, shop offers and cue requests, plus helpers that price cue resales
 * and map total experience to a level.
 */
using System;

namespace TalnoVan.Network;
public sealed record AccountSession(string Token, DateTimeOffset ExpiresAt, AccountView Account);
public sealed record ShopOffer(string CueId, string Name, int Aim, int Power, int Spin, string Currency, int Price);
public sealed record PurchaseRequest(string CueId, string RequestId, int ExpectedPrice = -1, string? ExpectedCurrency = null);
public sealed record EquipRequest(string CueId);
public sealed record SellRequest(string CueId, string RequestId, long ExpectedPrice = -1);
/// <summary>
/// Negative prices count as zero; 50 premium becomes 5,000 chips, of which 40 percent, 2,000, is
/// paid.
/// </summary>
public static class CueResale { public const int PremiumToChips=100, Percent=40; public static long Chips(int price, string currency) => Math.Max(0L,price)*(currency=="premium" ? PremiumToChips : 1)*Percent/100; }
public static class ExperienceProgression {
 public const long MaximumRequirement=10_000_000;
 /// <summary>
 /// Doubles from 5,000 at level 3 to 5,120,000 at level 13; level 14 onward costs the cap.
 /// </summary>
 public static long Required(int currentLevel)=>currentLevel<=1 ? 1_000 : currentLevel==2 ? 2_500 : currentLevel>=14 ? MaximumRequirement : Math.Min(MaximumRequirement,5_000L<<currentLevel-3);
 /// <summary>
 /// 3,600 experience yields level 3 with 100 of 5,000; past 14, each 10,000,000 adds a level,
 /// capped so the level fits an int.
 /// </summary>
 public static (int level,long progress,long required) At(long experience){var remaining=Math.Max(0L,experience);var level=1;while(level<14&&remaining>=Required(level))remaining-=Required(level++);if(level==14){var extra=Math.Min(2_147_483_633L,remaining/MaximumRequirement);level+=(int)extra;remaining-=extra*MaximumRequirement;}return (level,remaining,Required(level));}
 /// <summary>
 /// Unlisted tables return long.MaxValue.
 /// </summary>
 public static long TableRequirement(int table)=>table switch{1=>1_000,2=>2_500,3=>5_000,4=>10_000,5=>25_000,6=>50_000,7=>100_000,8=>250_000,_=>long.MaxValue};
}
public sealed record AvatarBodyPoint(float X,float Y);
