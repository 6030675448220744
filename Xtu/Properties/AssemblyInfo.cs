using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#if ( UNIT_TEST )
[assembly: InternalsVisibleTo("HardwareServices.UnitTest")]
#endif
[assembly: InternalsVisibleTo("IccServices")]
[assembly: CLSCompliant(true)]
[assembly: ComVisible(false)]
