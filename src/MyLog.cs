/*
 * Passes each log message unchanged to Debug.Log, adding nothing else.
 */
using UnityEngine;

public static class MyLog
{
    public static void Log(string message)
    {
        Debug.Log(message);
    }
}
