function OpenWindow(url, name) {
    window.open(url, name);
}
