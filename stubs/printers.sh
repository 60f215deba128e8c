#!/bin/sh
# Stand-in printers for this machine: CUPS stands in for the Windows spooler and the label
# printers. Starts cupsd (no systemd here) and adds two queues that write what they print where it
# can be read, under $PA3_PRINTER_OUT (default /var/tmp/pa3-printers):
#   Zebra_Label  a label printer (CUPS's sample Zebra driver): PostScript from PrintDocument comes
#                out as ZPL, raw documents pass through unchanged; writes Zebra_Label.out (each job
#                replaces the last).
#   Label_PDF    a PDF printer (cups-pdf): one PDF file a job in pdf/.
# Needs root and `apt install cups printer-driver-cups-pdf`. Safe to run again.
set -e
out=${PA3_PRINTER_OUT:-/var/tmp/pa3-printers}
mkdir -p "$out/pdf" /run/cups
chmod 777 "$out" "$out/pdf"

grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
sed -i "s|^#\?Out .*|Out $out/pdf|" /etc/cups/cups-pdf.conf

running() { lpstat -r 2>/dev/null | grep -q '^scheduler is running'; }
running || cupsd
i=0
until running; do
    i=$((i + 1)); [ $i -lt 50 ] || { echo "cupsd did not start" >&2; exit 1; }
    sleep 0.2
done

ppd=$(mktemp)
/usr/lib/cups/daemon/cups-driverd cat drv:///sample.drv/zebra.ppd > "$ppd" 2>/dev/null
echo '*cupsFilter: "application/vnd.cups-raw 0 gziptoany"' >> "$ppd"
lpadmin -p Zebra_Label -v "file://$out/Zebra_Label.out" -P "$ppd" -E
rm -f "$ppd"

lpadmin -p Label_PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -E
lpstat -p
