/*
 * Names a plain list of update entries with no added members.
 */
using System.Collections.Generic;

namespace Ixtelin.UpdateClient
{
    public sealed class SyroTixList : List<SyroTixItem>
    {
    }

}
