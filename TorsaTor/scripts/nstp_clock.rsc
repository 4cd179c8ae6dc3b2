# tp-clock - clock guard, run at boot and every hour by the tp-clock scheduler
# (MikrotikClient.InstallExpiryAutomation). The installer sets the time zone, NTP servers and
# cloud time once; this keeps them so. Voucher stamps (-da:/-ex:) are the router's local wall
# time, so a wrong clock or zone would expire vouchers early or late.

# Keep the zone the installer chose: autodetect could move it after the vouchers were stamped.
:do { /system clock set time-zone-autodetect=no } on-error={}
# NTP first, cloud time as the fallback source, as the installer set them.
:do { /system ntp client set enabled=yes } on-error={}
:do { /ip cloud set update-time=yes } on-error={}

# Most boards have no battery clock: after a power loss wait up to a minute for NTP, then ask
# the cloud for the time instead.
:local synced false
:for n from=1 to=12 do={
  :if (!$synced) do={
    :do {
      :if ([/system ntp client get status] = "synchronized") do={ :set synced true }
    } on-error={}
    :if (!$synced) do={ :delay 5s }
  }
}
:if (!$synced) do={ :do { /ip cloud force-update } on-error={} }
