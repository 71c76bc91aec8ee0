using System;

namespace AOA.Example
{
    // 호스트 프로그램의 몫: 연결하고, 인자마다 보내고, 기록을 보여준다
    public static class Program
    {
        public static void Main(string[] args)
        {
            AOAManager.Connect();
            foreach (string msg in args)
            {
                AOAManager.SendData(msg);
            }
            // The log is newest line first, kept to about 8000 characters.
            Console.Write(Global.Current.AOAHistory);
        }
    }
}
