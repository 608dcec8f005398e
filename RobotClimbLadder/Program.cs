/*
 * Drives a robot through a fixed, scripted ladder climb. Main connects using three command-line
 * values, then issues joint moves and wheel commands strictly in sequence, with no sensing or
 * branching. Two helpers replay mirrored move sequences on joints 91–95 and 96–100, and Drive sets
 * both motors to one speed. Order matters because each pose starts from the one before, and motors
 * started by Drive keep running until StopAllMotor.
 */
using FensaVo.Driver;

namespace RobotClimbLadder
{
    class Program : RobotDriver
    {
        static void Main(string[] args)
        {
            #region robot環境
            // Needs at least three arguments, and the third must parse as an int, or Main throws
            // before any movement.
            Init(args[0], args[1], int.Parse(args[2]));
            ///初始化環境

            Sleep(100);
            //伸直
            SetJointsSimTime(500, 92, 40, 93, 40);
            SetJointsSimTime(500, 91, 85);
            SetJointsSimTime(500, 92, -35, 93, -35);
            SetJointsSimTime(500, 94, -50, 95, 50);
            SetJointsSimTime(500, 97, -40, 98, -40);
            SetJointsSimTime(500, 96, -95);
            SetJointsSimTime(500, 97, 35, 98, 35);
            SetJointsSimTime(500, 96, -85, 99, 50, 100, -50);
            SetJointsSimTime(500, 93, -70, 98, 70);
            Sleep(100);



            //左腳收起
            Drive(1);
            // The motors started by Drive(1) keep running through this 3000 ms move and stop only
            // on the next line.
            SetJointsSimTime(3000, 93, -120, 98, 120, 91, 80, 96, -80, 92, 20, 97, -20);
            StopAllMotor();
            SetJointsSimTime(500, 94, -30, 95, 10);
            SetJointsSimTime(500, 91, 179);
            SetJointsSimTime(500, 94, 0, 95, 0, 93, -70);
            SetJointsSimTime(500, 91, 150, 92, -30);
            Sleep(100);



            //放↑
            SetJointsSimTime(500, 91, 110);
            SetJointsSimTime(500, 94, -50, 95, 50);
            SetJointsSimTime(500, 99, 20, 100, -10);
            SetJointsSimTime(500, 96, -179);
            SetJointsSimTime(500, 99, 0, 100, 0, 98, 70);
            SetJointsSimTime(500, 96, -150, 97, 30);
            Sleep(100);



            //右手放
            SetJointsSimTime(500, 96, -110);
            SetJointsSimTime(500, 99, 50, 100, -50);


            /***************左腳離開前進*********/
            Drive(1);
            SetJointsSimTime(2000, 93, -150, 98, 150);
            StopAllMotor();



            /**************握梯子收右腳放左腳************/
            Drive(-3);
            SetJointsSimTime(2000, 101, -70, 104, 70, 102, 40, 105, -40);
            StopAllMotor();



            /****************右腳離開梯子向前行*********/
            Drive(2);
            SetJointsSimTime(1000, 93, -80, 98, 80, 91, 40, 96, -40);
            StopAllMotor();


            /****************伸左腳離開梯子************/
            Drive(2);
            SetJointsSimTime(2000, 92, 30, 97, -30);
            StopAllMotor();

            // One left-then-right pass runs before the loop, so with the nine loop passes there
            // are ten in all.
            left();
            right();


            /*******************右腳向前***************/
            Drive(2);
            SetJointsSimTime(1000, 102, 120, 105, -120);
            SetJointsSimTime(2000, 92, 30, 97, -30);
            StopAllMotor();

            // Each of the nine passes replays both helpers, the joint 92/97 move and then a
            // one-second pause.
            for (int i = 0; i < 9; i++)
            {
                left();
                right();
                SetJointsSimTime(2000, 92, 30, 97, -30);
                Sleep(1000);
            }
            /************舉左手********/
            SetJointsSimTime(500, 102, 150);
            Sleep(100);
            // Five passes swap joints 102 and 105 between 110 and 150 (105 negated), and each pass
            // ends with 102 back at 150.
            for (int i = 0; i < 5; i++)
            {
                SetJointsSimTime(500, 105, -150, 102, 110);
                Sleep(100);
                SetJointsSimTime(500, 105, -110, 102, 150);
            }

            #endregion
        }

        #region 左右手
        /// <summary>
        /// Sets joints 91–95, and right() repeats the steps on 96–100 with mirrored signs, e.g.
        /// 91→90 here versus 96→-90 there.
        /// </summary>
        static void left()
        {
            SetJointsSimTime(500, 94, -30, 95, 10);
            SetJointsSimTime(500, 91, 90);
            SetJointsSimTime(500, 94, 0, 95, 0, 93, -80);
            SetJointsSimTime(500, 91, 70, 92, -50);
            Sleep(100);
            SetJointsSimTime(500, 91, 10, 92, -70);
            SetJointsSimTime(500, 94, -55, 95, 55);
        }

        static void right()
        {
            SetJointsSimTime(500, 99, 10, 100, -30);
            SetJointsSimTime(500, 96, -90);
            SetJointsSimTime(500, 99, 0, 100, 0, 98, 80);
            SetJointsSimTime(500, 96, -70, 97, 50);
            Sleep(100);
            SetJointsSimTime(500, 96, -10, 97, 70);
            SetJointsSimTime(500, 99, 55, 100, -55);
        }
        #endregion
        /// <summary>
        /// Used by both Drive overloads, so changing one retargets every Drive call.
        /// </summary>
        const int ID1 = 1;
        const int ID2 = 2;

        #region DRIVE
        /// <summary>
        /// Sets both motors to the same speed and returns at once, so the caller must stop them
        /// later.
        /// </summary>
        static void Drive(int speed)
        {
            SetMotor(ID1, speed);
            SetMotor(ID2, speed);
        }

        /// <summary>
        /// Blocks for time via Sleep, then stops all motors itself.
        /// </summary>
        static void Drive(int speed, int time)
        {
            SetMotor(ID1, speed);
            SetMotor(ID2, speed);
            Sleep(time);
            StopAllMotor();
        }
        #endregion
    }
}
