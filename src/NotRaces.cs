/*
 * Identifiers for races, forms and attack kinds as enums with explicit integer values; RaceId and
 * FormId reserve None = 0 as their empty value.
 */
namespace NotRaces
{
    public enum RaceId
    {
        None = 0,
        Human = 1,
        Werewolf = 2,
        Dragonborn = 3,
        Trollkin = 4,
        Loxkin = 5
    }

    public enum FormId
    {
        None = 0,
        Fenring = 1,
        Drake = 2,
        Moder = 3,
        Troll = 4,
        Lox = 5,
        Wolf = 6,
        Ulv = 7,
        Cultist = 8,
        Asksvin = 9,
        Fader = 10
    }

    public enum AttackKind
    {
        Melee = 0,
        Leap = 1,
        Stomp = 2,
        Projectile = 3
    }
}
