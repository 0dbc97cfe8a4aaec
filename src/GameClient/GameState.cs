/*
 * Names the client's two states: main menu and in-game.
 */
namespace GameClient
{
    public enum GameState
    {

        MainMenu,
        InGame

    }
}
