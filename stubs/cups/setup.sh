#!/bin/sh
# Stand-in for a printer (a device): a CUPS queue, APS_Test_Printer, whose jobs land as files in a
# folder (default /var/spool/aps-printer), each named job-<id>.prn. Installs the folder backend,
# starts cupsd when it is not running and adds the queue as the default printer.
set -e
OUT=${1:-/var/spool/aps-printer}
mkdir -p "$OUT"
cat > /usr/lib/cups/backend/folder <<'SCRIPT'
#!/bin/sh
# CUPS backend: folder:/path writes each job to /path/job-<id>.prn
if [ $# -eq 0 ]; then echo 'direct folder "Unknown" "Jobs to a folder"'; exit 0; fi
dir=${DEVICE_URI#folder:}
if [ -n "$6" ]; then cp "$6" "$dir/job-$1.prn"; else cat > "$dir/job-$1.prn"; fi
SCRIPT
chmod 700 /usr/lib/cups/backend/folder
running() { lpstat -r 2>/dev/null | grep -q "scheduler is running"; }
if ! running; then
    cupsd
    for i in $(seq 1 50); do running && break; sleep 0.2; done
fi
lpadmin -p APS_Test_Printer -E -v "folder:$OUT" -m drv:///sample.drv/generic.ppd
lpadmin -d APS_Test_Printer
