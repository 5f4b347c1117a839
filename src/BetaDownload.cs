namespace DownloadFirmware {
    
}
