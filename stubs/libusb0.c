/* Stand-in for libusb-win32's driver installer (libusb0.dll), which only Windows has.
 * usb_install_driver_np takes the INF file's path as Windows gives it ('\' as separator)
 * and returns 0 when that file can be read and names a USB device, a negative number otherwise. */
#include <stdio.h>
#include <string.h>

int usb_install_driver_np (const char *inf_file)
{
	char path[4096], line[1024];
	char *c;
	FILE *inf;
	int ret = -1;

	strncpy (path, inf_file, sizeof path - 1);
	path[sizeof path - 1] = '\0';
	for (c = path; *c; c++)
		if (*c == '\\')
			*c = '/';
	inf = fopen (path, "r");
	if (inf == NULL)
		return -1;
	while (ret != 0 && fgets (line, sizeof line, inf))
		if (strstr (line, "USB\\VID_"))
			ret = 0;
	fclose (inf);
	return ret;
}
