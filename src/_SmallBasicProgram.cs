/*
 * Runs a side-scrolling game in the Small Basic graphics window: a white square sits at the
 * bottom, a red block slides in from the right, and the Space key starts a jump. The main loop
 * repeats move, draw, collision check, score and a 20 ms pause until gameover ends the program.
 * All state lives in static fields shared by the loop routines and the key handler.
 */
using Microsoft.SmallBasic.Library;
using Microsoft.SmallBasic.Library.Internal;

sealed class _SmallBasicProgram
{
    static Primitive playersize;
    static Primitive playerx;
    static Primitive playery;
    static Primitive gravity;
    static Primitive jumppower;
    static Primitive score;
    static Primitive speed;
    static Primitive isjumping;
    static Primitive gapheight;
    static Primitive obstaclewidth;
    static Primitive obstacleheight;
    static Primitive obstaclex;
    static Primitive obstacley;
	
    static void Main() => _Main();

    static void _Main()
    {
        SmallBasicApplication.BeginProgram();
        GraphicsWindow.Title = "Geometry Dash";
        GraphicsWindow.BackgroundColor = "Black";
        playersize = 20;
        playerx = 50;
        playery = (GraphicsWindow.Height - playersize);
        gravity = 2;
        jumppower = 20;
        score = 0;
        speed = 10;
        isjumping = "False";
        createplayer();
        gapheight = 150;
        obstaclewidth = 40;
        obstacleheight = 300;
        obstaclex = GraphicsWindow.Width;
        obstacley = ((GraphicsWindow.Height - obstacleheight) - gapheight);
        GraphicsWindow.KeyDown += onkeydown;
        while (Primitive.ConvertToBoolean("True")) {
            // moveplayer clears the window, so the obstacle and score have to be drawn after it in
            // each tick or they vanish.
            moveplayer();
            moveobstacle();
            checkcollision();
            updatescore();
            Program.Delay(20);
            if ((playery > GraphicsWindow.Height)) {
                gameover();
            }
        }
        TextWindow.PauseIfVisible();
        SmallBasicApplication.EndProgram();
    }
	
    static void createplayer()
    {
        GraphicsWindow.BrushColor = "White";
        GraphicsWindow.FillRectangle(playerx, playery, playersize, playersize);
    }
	
    static void moveplayer()
    {
        // Each tick lifts the player by jumppower, then gravity takes 2 off it (20, 18, … 0, −2
        // …), so the square peaks 110 pixels up after 10 ticks and lands after 21.
        if ((isjumping == "True")) {
            playery = (playery - jumppower);
            jumppower = (jumppower - gravity);
            if (((playery + playersize) >= GraphicsWindow.Height)) {
                isjumping = "False";
                playery = (GraphicsWindow.Height - playersize);
                jumppower = 20;
            }
        }
        GraphicsWindow.Clear();
        createplayer();
    }

    static void moveobstacle()
    {
        obstaclex = (obstaclex - speed);
        // Wraps back to the right edge only once the block's right side has passed x = 0, that is,
        // when it is fully off-screen.
        if (((obstaclex + obstaclewidth) < 0)) {
            obstaclex = GraphicsWindow.Width;
            obstacley = ((GraphicsWindow.Height - obstacleheight) - gapheight);
        }
        GraphicsWindow.BrushColor = "Red";
        GraphicsWindow.FillRectangle(obstaclex, obstacley, obstaclewidth, obstacleheight);
    }
	
    static void checkcollision()
    {
        if (((playerx + playersize > obstaclex) && (playerx < (obstaclex + obstaclewidth)))) {
            // The 300-pixel block with the 150-pixel gap under it leaves the gap from Height−150
            // to Height, so the game ends if the player's top is above Height−150 or its bottom is
            // below Height.
            if (((playery < (obstacley + obstacleheight)) || ((playery + playersize) > ((obstacley + obstacleheight) + gapheight)))) {
                gameover();
            }
        }
    }
	
    static void updatescore()
    {
        // Counts loop ticks, not obstacles passed.
        score = (score + 1);
        GraphicsWindow.BrushColor = "yellow";
        GraphicsWindow.DrawText(20, 70, ("Score: " + score));
    }
	
    static void gameover()
    {
        GraphicsWindow.Clear();
        GraphicsWindow.BrushColor = "White";
        GraphicsWindow.FontSize = 40;
        GraphicsWindow.DrawText(100, 200, "Game Over");
        GraphicsWindow.FontSize = 20;
        GraphicsWindow.DrawText(100, 300, ("Final Score: " + score));
        Program.End();
    }

    static void onkeydown()
    {
        // Pressing Space during a jump changes nothing, because jumppower is not reset here.
        if ((GraphicsWindow.LastKey == "Space")) {
            isjumping = "True";
        }
    }
}
