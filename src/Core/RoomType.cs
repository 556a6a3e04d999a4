/*
 * Classifies rooms by purpose, such as combat, shop or boss.
 */
namespace AshesOfGrace.Core;

public enum RoomType
{
    Combat,
    Treasure,
    Shop,
    Boss
}
