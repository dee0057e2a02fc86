/* Stand-in for Windows' shell32.dll, so that FileAssociationChanger runs under Mono on Linux.
   There is no Explorer here to refresh: SHChangeNotify only reports the notice on standard error. */
#include <stdio.h>

void SHChangeNotify(int wEventId, unsigned int uFlags, void *dwItem1, void *dwItem2)
{
    fprintf(stderr, "SHChangeNotify: event 0x%08X, flags 0x%04X\n", (unsigned int)wEventId, uFlags);
}
