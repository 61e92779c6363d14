/*
 * Settings that hold a list of sender ids as Guids.
 */
using DravaZo.GlobalVariables;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithSenders
    {
        List<Guid> Senders { get; set; }
    }
}
