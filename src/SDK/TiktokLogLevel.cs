/*
 * Log verbosity levels for the TikTok SDK, from None up to Verbose.
 */
using System.Runtime.CompilerServices;
using Unity.Services.Vivox;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SDK
{
    public enum TiktokLogLevel
    {
        None,
        Info,
        Warn,
        Debug,
        Verbose
    }
}
