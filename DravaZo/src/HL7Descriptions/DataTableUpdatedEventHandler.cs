/*
 * Event handler shape for data table updates: a sender and plain EventArgs.
 */
using System;

namespace DravaZo.HL7Descriptions
{
    public delegate void DataTableUpdatedEventHandler(Object sender, EventArgs e);
}
