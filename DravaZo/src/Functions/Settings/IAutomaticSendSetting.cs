/*
 * Settings for automatic sending: a delay as a TimeSpan and the flags MoveStatic, MoveNext and
 * InfinateLoop.
 */
using System;

namespace DravaZo.Functions.Settings
{
    public interface IAutomaticSendSetting : ISetting
    {
        TimeSpan Delay { get; set; }
        bool MoveStatic { get; set; }
        bool MoveNext { get; set; }
        bool InfinateLoop { get; set; }
    }

}
